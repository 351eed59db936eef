namespace SysInfoWpf.Services.SoftwareCenter.Install;

/// <summary>
/// Auto-retry policy for spotty links. A single flaky edge node can end a large download with
/// a transport error that a later attempt would get past. Pure logic.
/// </summary>
public static class DownloadRetry
{
    /// <summary>Retries after the first attempt — 3 more (4 tries). More than that just hides a dead link for minutes.</summary>
    public const int MaxRetries = 3;

    /// <summary>
    /// Only a recoverable network drop AFTER real progress deserves another round: a timeout,
    /// an unresolved host, or bytes that stopped arriving mid-file. An HTTP error status
    /// (404/403), a hash mismatch, "cancelled" or "too small" are final — retrying would just
    /// burn minutes on a file that will still be wrong. <paramref name="attempt"/> is 0-based
    /// (0 = the first attempt has already failed).
    /// </summary>
    /// <example>ShouldRetry(0, networkDrop: true, progressed: true) → true (one more try)</example>
    /// <example>ShouldRetry(3, networkDrop: true, progressed: true) → false (retries used up)</example>
    public static bool ShouldRetry(int attempt, bool networkDrop, bool progressed)
        => networkDrop && progressed && attempt >= 0 && attempt < MaxRetries;

    /// <summary>
    /// Back-off before retry <paramref name="attempt"/> (0-based): a short rest so a congested
    /// link or a rate-limited proxy gets room to clear, without holding the queue: 2s, 4s, 8s.
    /// </summary>
    public static TimeSpan Delay(int attempt) => TimeSpan.FromSeconds(2 << Math.Clamp(attempt, 0, 4));
}
