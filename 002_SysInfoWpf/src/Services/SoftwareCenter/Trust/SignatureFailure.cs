namespace SysInfoWpf.Services.SoftwareCenter.Trust;

/// <summary>Authenticode failure class of a downloaded file; None when the signature is valid.</summary>
public enum SignatureFailure
{
    None,
    NoSignature,
    BadSignature,
    ChainError,
    Revoked,
}
