namespace SysInfoWpf.Services.Partition;

/// <summary>
/// Guards that a disk number still names the same physical disk, through
/// <see cref="DiskFingerprint"/>: an operation queued for one disk must never run on another.
/// </summary>
public static class DiskIdentity
{
    /// <summary>True when both identities name the same disk (a fingerprint match).</summary>
    public static bool Same(string? expected, string? actual)
    {
        if (string.IsNullOrWhiteSpace(expected) || string.IsNullOrWhiteSpace(actual)) return false;
        if (string.Equals(expected, actual, StringComparison.Ordinal)) return true;
        return DiskFingerprint.Match(expected, actual).Ok;
    }

    /// <summary>
    /// Throws when the disk now at <paramref name="disk"/> is not the expected one. An empty
    /// expected id (queued before ids were known) is not checked; an empty actual id fails closed.
    /// </summary>
    public static void Require(string? expected, string? actual, int disk)
    {
        if (string.IsNullOrWhiteSpace(expected)) return;
        if (string.IsNullOrWhiteSpace(actual))
            throw new InvalidOperationException($"Không xác định được ổ {disk} - dừng để bảo vệ dữ liệu.");
        var r = DiskFingerprint.Match(expected, actual);
        if (!r.Ok)
            throw new InvalidOperationException($"Ổ số {disk} không còn là ổ lúc xếp hàng ({r.Why}) - dừng để bảo vệ dữ liệu.");
    }
}
