namespace SysInfoWpf.Services.SoftwareCenter.Health;

/// <summary>Why a signed availability document was refused or ignored; None when accepted.</summary>
public enum AvailabilityError
{
    None,
    Off,
    AdminDisabled,
    BadEnvelope,
    BadPayload,
    BadSignature,
    UnknownKid,
    RevokedKid,
    ForbiddenField,
    CatalogMismatch,
    Expired,
    NotYetValid,
    TtlTooLong,
    TooMany,
    Replay,
}
