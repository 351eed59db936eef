/*
 * Debounces an idle or busy signal into a Suspended flag. The first Update adopts the idle value
 * at once. After that, suspending needs idle reported continuously for enterIdleMs, and resuming
 * needs busy reported continuously for resumeMs, timed by the caller's nowMs.
 */
namespace SysInfoWpf;

internal sealed class GpuTelemetryGate
{
    private readonly int _enterIdleMs;
    private readonly int _resumeMs;
    /// <summary>
    /// A value of -1 means no idle or busy timer is running.
    /// </summary>
    private long _idleSinceMs = -1;
    private long _busySinceMs = -1;

    public GpuTelemetryGate(int enterIdleMs, int resumeMs)
    {
        _enterIdleMs = enterIdleMs;
        _resumeMs = resumeMs;
    }

    public bool Decided { get; private set; }

    public bool Suspended { get; private set; }

    /// <summary>
    /// Returns true only on the call where Suspended flips. With enterIdleMs 5000, idle at 1000
    /// starts the timer and idle at 6000 suspends; a busy call in between resets it.
    /// </summary>
    public bool Update(bool idle, long nowMs)
    {
        var was = Suspended;

        if (!Decided)
        {
            Decided = true;
            Suspended = idle;
            _idleSinceMs = _busySinceMs = -1;
            return Suspended != was;
        }

        if (!Suspended)
        {
            _busySinceMs = -1;
            if (idle)
            {
                if (_idleSinceMs < 0)
                {
                    _idleSinceMs = nowMs;
                }
                else if (nowMs - _idleSinceMs >= _enterIdleMs)
                {
                    Suspended = true;
                    _idleSinceMs = -1;
                }
            }
            else
            {
                _idleSinceMs = -1;
            }
        }
        else
        {
            _idleSinceMs = -1;
            if (!idle)
            {
                if (_busySinceMs < 0)
                {
                    _busySinceMs = nowMs;
                }
                else if (nowMs - _busySinceMs >= _resumeMs)
                {
                    Suspended = false;
                    _busySinceMs = -1;
                }
            }
            else
            {
                _busySinceMs = -1;
            }
        }

        return Suspended != was;
    }
}
