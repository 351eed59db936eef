namespace SysInfoWpf.Services.SoftwareCenter;

/// <summary>Why a signed catalog envelope was refused; None when accepted.</summary>
public enum CatalogTrustError
{
    None,
    BadEnvelope,
    BadPayload,
    NoKey,
    BadSignature,
    CryptoFailed,
    UnsupportedSchema,
    Expired,
    NotYetValid,
    ValidityTooLong,
    Rollback,
}
