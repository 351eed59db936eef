namespace SysInfoWpf.Services;

/// <summary>Outcome of offering a signed policy document from the server (VersionPolicy.TryAccept).</summary>
public enum VpAcceptResult
{
    Accepted,
    Empty,
    BadSignature,
    Malformed,
    Replayed,
    Stale,
}
